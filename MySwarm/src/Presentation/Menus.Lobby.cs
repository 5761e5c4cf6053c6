using System;
using System.Collections.Generic;
using MySwarm.App;
using MySwarm.Meta;
using MySwarm.Net;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.UIElements;

using Text = UnityEngine.UIElements.Label;


namespace MySwarm.Presentation;

public sealed partial class Menus : MonoBehaviour
{
    /// <summary>
    /// A negative kind is an open seat. Recording ChangeAt restarts the hero's pop-in in
    /// AnimateLobby, so any reassignment, even of the same hero, plays the entrance again.
    /// </summary>
    private void ShowSeatHero(SeatCard c, int kind, float now)
    {
        c.Kind = kind;
        c.ChangeAt = now;
        c.Empty.EnableInClassList("hidden", kind >= 0);
        c.Player.EnableInClassList("hidden", kind < 0);
        c.Hero.EnableInClassList("hidden", kind < 0);

        if (kind < 0)
        {
            c.Art.Show(null, Vector2.zero, 1f, 0.3f);
            return;
        }

        HeroInfo info = HeroKits.Of((HeroKind)kind);
        Color tint = HeroColors[kind];
        // An empty seat clears the art at scale 1. A hero is drawn at 1.22 and framed on its face
        // point.
        c.Art.Show(HeroArtOf(kind), HeroFaces[kind], 1.22f, 0.3f);
        SetText(c.Role, info.Role.ToUpperInvariant());
        c.Role.style.color = tint;
        SetText(c.HeroName, info.Name.ToUpperInvariant());
        c.HeroName.style.textShadow = new TextShadow { offset = new Vector2(4f, 5f), blurRadius = 0f, color = Deep(tint) };
        FitSeatName(c);

        for (int i = 0; i < c.Pips.Length; i++)
            c.Pips[i].EnableInClassList("hs-diff-pip--on", i < info.Difficulty);
        // Pips light for every index below Difficulty. The name lookup is clamped to 1..3, so a
        // difficulty of 0 or 5 still finds a name.
        SetText(c.DiffText, HeroGuide.DifficultyNames[Mathf.Clamp(info.Difficulty, 1, 3)]);
        c.Change.SetTint(tint);
    }

    private void AnimateLobby(Page page, float now)
    {
        float dt = Time.unscaledDeltaTime;
        float since = now - _lobbyOpenAt;

        // Openings are clips, never settled states: each of these elements only
        // declares its finished rest and the element remembers its own place, so
        // the same call animates the open, the hover and the state change - there
        // is no second rendering of any of it.
        _lobbyTint = Color.Lerp(_lobbyTintFrom, _lobbyTintTo, Ease((now - _lobbyTintAt) / SumXpDelay));
        Color tint = _lobbyTint;
        _lobbyGlow.Tint = tint;
        _lobbyMotes.Tint = tint;
        _lobbyMotes.Tick(dt);
        _lobbyStreak.SetFill(tint);
        _lobbyBack.style.opacity = Ease(since / 0.5f);
        Slide(_lobbyHead, since, 0.02f, 0.4f, 0f, -30f);
        Slide(_lobbyStreak, since, 0.1f, 0.4f, -80f, 0f);
        Slide(_lobbyCodeBox, since, 0.06f, 0.4f, 60f, 0f);
        Slide(_lobbyButtons, since, 0.3f, 0.4f, 0f, 60f);
        Slide(_lobbyHint, since, 0.36f, 0.4f, -40f, 0f);

        for (int i = 0; i < _seats.Length; i++)
        {
            SeatCard c = _seats[i];
            bool focused = !c.Item.Off && page.Shown && page.Focus == page.Items.IndexOf(c.Item);
            // Cards are dealt left to right, each 0.07s after the last, starting 0.08s after the
            // lobby opens and lasting 0.45s. Seat 2 starts at 0.22s and lands at 0.67s.
            float deal = Ease((since - 0.08f - 0.07f * i) / 0.45f);
            float arrive = Mathf.Clamp01((now - c.JoinAt) / 0.45f);
            // A newly joined player's card swells 6% and settles over 0.45s. Absent seats never
            // swell.
            float swell = c.Present ? 0.06f * (1f - Ease(arrive)) : 0f;
            float target = 1f + swell + (focused ? 0.02f : 0f);

            // Open seats stay at 55% opacity once dealt.
            c.Root.style.opacity = deal * (c.Present ? 1f : 0.55f);
            // The focused card rises by CardGap above the deal offset.
            c.Root.style.translate = new Translate(0f, 140f * (1f - deal) - (focused ? CardGap : 0f));
            c.Root.style.scale = new Scale(new Vector2(target, target));

            if (c.Kind < 0)
            {
                c.Art.SetLine(SeatEmptyLine, 2f);
                c.Art.Flash = 0f;
                c.Art.Sweep = -1f;
                // One slow shared breath for every open seat - they are one thing,
                // not four, until someone takes one.
                float breath = 0.5f + 0.5f * Mathf.Sin(now * 2.4f + i);
                c.EmptyMark.style.opacity = SumXpDelay + 0.4f * breath;
            }
            else
            {
                Color seat = HeroColors[c.Kind];
                // The local player's seat is recognised by its class, so this depends on whoever
                // adds "lb-seat--me".
                bool me = c.Root.ClassListContains("lb-seat--me");
                // Outline priority: own seat in full hero colour at 3.5 wide, then the focused
                // seat in white, then other seats in hero colour at 45% alpha.
                c.Art.SetLine(me ? seat : focused ? Color.white : Alpha(seat, 0.45f), me ? 3.5f : 2f);

                float age = now - c.ChangeAt;
                float pop = Ease(age / 0.4f);
                c.Art.style.opacity = pop;
                c.Art.style.translate = new Translate(50f * (1f - pop), 0f);
                // The new hero's trace rides in under the name.
                c.Art.Sweep = age < 0.8f ? Mathf.Clamp01((age - 0.06f) / SumXpFill) : -1f;
                c.Art.SweepColor = Color.Lerp(seat, Color.white, SumXpFill);
                c.Art.Flash = 0.7f * (1f - Ease(arrive));

                float name = Ease((age - 0.08f) / 0.3f);
                c.HeroName.style.opacity = name;
                // The name starts 22% larger and shrinks quadratically as it fades in. At half
                // faded in it is 1.055.
                float grow = 1f + 0.22f * (1f - name) * (1f - name);
                c.HeroName.style.scale = new Scale(new Vector2(grow, grow));
                Slide(c.Role, age, 0.04f, 0.3f, -30f, 0f);
            }
        }

        Plate start = (Plate)_startItem.Root;
        // Focus must be a valid index into Items here.
        bool onStart = page.Shown && page.Items[page.Focus] == _startItem;
        start.SetFill(_startItem.Off ? WaitFill : onStart ? Color.Lerp(tint, Color.white, SumXpDelay) : tint);
        // The button's own pulse means only "press me"; it stays dark while
        // the start is not available.
        float breathe = 0.5f + 0.5f * Mathf.Sin(now * 3.6f);
        // The glow breathes between 0.16 and 0.40 alpha, and is fully transparent while the start
        // is unavailable.
        _startGlow.SetFill(new Color(tint.r, tint.g, tint.b, _startItem.Off ? 0f : 0.16f + 0.24f * breathe));
    }

    private Item AddField(Page page, VisualElement parent, string label, Field field)
    {
        Item item = new() { Root = Panel(parent, "option net-field") };
        Text(item.Root, "option-label", label);
        field.Value = Text(item.Root, "net-field-text bold-i", "");
        item.Field = field;
        item.Activate = () => field.Enter?.Invoke();
        page.Items.Add(item);
        return item;
    }

    /// <summary>
    /// Returning '\0' rejects the character. char.IsLetterOrDigit lets accented letters through.
    /// </summary>
    private static char PseudoChar(char c) => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_' or '.' or '\'' ? c : '\0';

    private static char CodeChar(char c)
    {
        // Upper-casing first means lower-case typing is accepted. Digits and Y are rejected as
        // well as the vowels.
        c = char.ToUpperInvariant(c);
        // No vowel: six random letters must never be able to spell something
        // rude, and matches made over voice chat are still made aloud.
        return RoomCode.Alphabet.IndexOf(c) < 0 ? '\0' : c;
    }
    /// <summary>
    /// ASCII letters, digits and '.', ':' and '-' only. That is enough for a host name or an
    /// address with a port.
    /// </summary>
    private static char RelayChar(char c) =>
        c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '.' or ':' or '-' ? c : '\0';

    private void BuildMulti()
    {
        Page page = NewPage(View.Multi, "menu--dim menu--center");
        page.Linear = true;
        Plate panel = Panel(page.Root, "menu-panel");
        Heading(panel, "Multijoueur");
        VisualElement col = Box(panel, "menu-col net-col");

        _pseudo = new Field { Max = 16, Placeholder = "Joueur", Filter = PseudoChar, Changed = () => _loop.SetPseudo(_pseudo.Text) };
        _code = new Field { Max = RoomCode.Length, Placeholder = "6 lettres", Filter = CodeChar, Enter = Join };
        _relay = new Field { Max = 64, Placeholder = "aucun", Filter = RelayChar, Changed = () => _loop.SetRelay(_relay.Text) };
        // These focus indices follow the order items are added below: 0 pseudo, 1 host, 2 code, 3
        // join, 4 relay, 5 back. Reordering the fields means updating them.
        _pseudo.Enter = () => SetFocus(page, 1);
        _relay.Enter = () => SetFocus(page, 5);

        AddField(page, col, "Pseudo", _pseudo);
        // Saving first keeps the pseudo and relay typed here in the profile before the match
        // starts.
        AddButton(page, col, "Héberger une partie", () => { _loop.Save(); _loop.HostGame(); }, "menu-button--wide");
        AddField(page, col, "Code", _code).Root.AddToClassList("net-field--code");
        AddButton(page, col, "Rejoindre", Join, "menu-button--wide");
        AddField(page, col, "Relais Internet", _relay);
        AddButton(page, col, "Retour", () => { _loop.LeaveGame(); _loop.Save(); _sub = View.None; }, "menu-button--wide");

        _netStatus = Text(panel, "menu-notice net-status", "");
        Text(panel, "menu-hint hint net-hint",
            "Sans relais, la partie se joue en réseau local. Tes amis tapent le code dans Rejoindre.");
    }

    private void Join() { _loop.Save(); _loop.JoinGame(_code.Text); }

    private void BuildNetPause()
    {
        Page page = NewPage(View.NetPause, "menu--dim menu--center");
        Plate panel = Panel(page.Root, "menu-panel");
        Heading(panel, "Menu");
        VisualElement col = Box(panel, "menu-col");
        AddButton(page, col, "Reprendre", () => _loop.Resume());
        AddButton(page, col, "Inventaire", () => Open(View.Inventory));
        AddButton(page, col, "Options", () => Open(View.Options));
        AddButton(page, col, "Quitter la partie", LeaveNetRun, out _netLeaveText);
        _netPauseHint = Text(panel, "menu-hint hint", "");
    }

    /// <summary>A match left in haste strands the other players without explanation,
    /// so leaving one takes two presses - the second within three seconds. The
    /// button asks for the confirmation meanwhile (RefreshNetPause).</summary>
    private void LeaveNetRun()
    {
        // A press after the three seconds have run out only re-arms the button; it does not leave.
        if (Time.unscaledTime < _netLeaveArmedUntil) _loop.LeaveNetRun();
        else _netLeaveArmedUntil = Time.unscaledTime + ConfirmSeconds;
    }

    /// <summary>
    /// A field takes what was typed this frame: the pasted buffer on Ctrl+V,
    /// Backspace always. Returns true when the frame's typing went to the field -
    /// typed characters belong to the field, and must not also be bindable keys.
    /// </summary>
    private bool EditField(Field f, InputReader input)
    {
        string before = f.Text;
        string typed = input.Typed;
        // A paste replaces whatever was typed in the same frame. A null clipboard counts as
        // nothing.
        if (input.PastePressed) typed = GUIUtility.systemCopyBuffer ?? "";
        // Erasing happens before appending, so Backspace plus a character in one frame replaces
        // the last character.
        if (input.ErasePressed && before.Length > 0) before = before[..^1];
        // Only kept characters count toward Max. Once the field is full, the rest of the input is
        // dropped.
        for (int i = 0; i < typed.Length && before.Length < f.Max; i++)
        {
            char kept = f.Filter(typed[i]);
            if (kept != '\0') before += kept;
        }
        // A frame with input still reports as consumed when nothing changed, such as a full field
        // or only rejected characters. The keys never fall through to bindings.
        if (before == f.Text) return input.ErasePressed || typed.Length > 0;
        f.Text = before;
        f.Changed?.Invoke();
        return true;
    }

    private void ShowField(Field f, bool focused)
    {
        // The caret blinks once a second and is visible 55% of the time.
        bool caret = focused && Mathf.Repeat(Time.unscaledTime, 1f) < 0.55f;
        // The trailing space stands in for the hidden caret so the text does not shift as it
        // blinks. The placeholder only shows when the field is empty and unfocused.
        string shown = f.Text.Length == 0 && !focused ? f.Placeholder : f.Text + (caret ? "_" : " ");
        SetText(f.Value, shown);
        f.Value.EnableInClassList("net-field-text--empty", f.Text.Length == 0 && !focused);
    }

    /// <summary>Fills the fields from the saved profile.</summary>
    private void OpenMulti()
    {
        _pseudo.Text = _loop.Profile.Pseudo ?? "";
        _relay.Text = _loop.Profile.Relay ?? "";
    }

    private void RefreshMulti(Page page)
    {
        ShowField(_pseudo, page.Items[page.Focus].Field == _pseudo);
        ShowField(_code, page.Items[page.Focus].Field == _code);
        ShowField(_relay, page.Items[page.Focus].Field == _relay);

        string notice;
        bool ours = false;
        Matchmaker m = _loop.Matching;
        if (m is { State: MatchState.Connecting })
        {
            // One to three dots, cycling twice a second. At 1.2s, (int)2.4 % 3 = 2, so three dots.
            string dots = new('.', 1 + (int)(Time.unscaledTime * 2f) % 3);
            notice = _loop.Hosting ? "Ouverture de la partie" + dots : "Recherche de la partie " + m.Code + dots;
        }
        else
        {
            notice = _loop.NetNotice;
            // Only a notice from the loop drops the busy style; the connecting text keeps it.
            ours = notice.Length > 0;
        }
        SetText(_netStatus, notice);
        _netStatus.EnableInClassList("net-status--busy", !ours);
        _netStatus.EnableInClassList("hidden", notice.Length == 0);
    }

    private void RefreshNetPause()
    {
        bool armed = Time.unscaledTime < _netLeaveArmedUntil;
        SetText(_netLeaveText, armed ? "Confirmer" : "Quitter la partie");
        bool host = _loop.Session is { IsHost: true };
        SetText(_netPauseHint, host ? "La partie continue. Si tu la quittes, elle s'arrête pour tout le monde."
                                  : "La partie continue pendant ce menu.");
    }

    /// <summary>A networked run's summary: why it ended, and each player's
    /// share of the team's damage.</summary>
    private void FillNetSummary()
    {
        World w = _loop.World;
        _sumTitle.text = w.Over ? "L'ÉQUIPE EST TOMBÉE" : "PARTIE INTERROMPUE";
        // The end reason shown is remembered, so RefreshSummary can refill the panel when NetEnd
        // changes after the summary opened.
        string notice = _shownNetEnd = _loop.NetEnd;
        // Who carried the fight is the one figure that survives losing: the run is
        // over either way, and each player's share of the damage says more than
        // the rows beneath it.
        double total = 0;
        for (int i = 0; i < w.TeamSize; i++) total += w.Team[i].DamageDealt;
        // The split is skipped for a solo run and when almost no damage was dealt, which also
        // keeps the division away from zero. With 300 and 100 dealt the split reads 75% and 25%.
        if (total > 0.5 && w.TeamSize > 1)
        {
            string split = "";
            for (int i = 0; i < w.TeamSize; i++)
                split += (i > 0 ? "     " : "") + _loop.HeroName(i) + " " + StatText.Format((float)(w.Team[i].DamageDealt / total), StatUnit.Percent);
            notice = (notice.Length > 0 ? notice + "\n" : "") + "Dégâts de l'équipe : " + split;
        }
        _sumNet.text = notice;
        _sumNet.EnableInClassList("hidden", notice.Length == 0);
    }

    private void RefreshSummary()
    {
        AnimateSummaryHero();
        bool net = _loop.IsNetRun;
        if (net && _loop.NetEnd != _shownNetEnd) FillNetSummary();
        // Three labels: "Rejouer" offline, back to the lobby while a session remains, the
        // multiplayer screen once it is gone.
        SetText(_replayText, !net ? "Rejouer" : _loop.Session != null ? "Retour au salon" : "Multijoueur");
        SetText(_menuText, net && _loop.Session != null ? "Quitter le salon" : "Menu");
    }

    private void Replay()
    {
        if (!_loop.IsNetRun)
        {
            // A demo run replays its demo card rather than starting a normal run.
            if (_loop.World != null && _loop.World.Config.Demo) _loop.StartDemo(_loop.DemoCard);
            else _loop.StartRun();
            return;
        }
        // With a room still open the middle button goes back to its lobby;
        // without one it lands on the multiplayer screen.
        if (_loop.Session != null) { _loop.BackToLobby(); return; }
        _loop.ShowTitle();
        // The phase change is taken here, or Resolve would drop the page asked for.
        _phase = _loop.Phase;
        _sub = View.Multi;
    }

    private void ToMenu()
    {
        // Leaving from the summary leaves the match as well.
        if (_loop.IsNetRun) _loop.LeaveGame();
        _sub = View.None;
        _loop.ShowTitle();
    }

    private void BuildPatchNotes()
    {
        Page page = NewPage(View.Patch, "menu--patch");
        page.Linear = true;
        Heading(page.Root, "Notes de patch");
        _patchBody = Box(page.Root, "pn-body");
        _patchList = Box(_patchBody, "pn-list");

        // The list is built once for whatever it may hold: new notes are
        // added by growing PatchNotes.All.
        int lines = 0;
        // The detail panel needs as many line rows as the longest note has.
        _patchEntries = new Item[PatchNotes.All.Length];
        for (int i = 0; i < PatchNotes.All.Length; i++)
        {
            PatchNote note = PatchNotes.All[i];
            lines = Mathf.Max(lines, note.Lines.Length);
            Plate row = Panel(_patchList, "pn-entry");
            Text(row, "pn-entry-version display", note.Version);
            VisualElement labels = Box(row, "pn-entry-names");
            Text(labels, "pn-entry-title bold-i", note.Title);
            Text(labels, "pn-entry-date semi-i", note.Date.ToUpperInvariant());
            // The loop variable is shared by every lambda, so each entry captures its own copy.
            int index = i;
            Item item = new() { Root = row, Activate = () => PickPatch(index) };
            page.Items.Add(item);
            _patchEntries[i] = item;
        }

        Plate detail = Panel(_patchBody, "pn-detail");
        _patchDetailBody = Box(detail, "pn-detail-body");
        VisualElement head = Box(_patchDetailBody, "pn-head");
        Plate chip = Panel(head, "pn-chip");
        _patchVersion = Text(chip, "pn-chip-text bold-i", "");
        _patchDate = Text(head, "pn-date semi-i", "");
        _patchTitle = Text(_patchDetailBody, "pn-title display", "");
        Panel(_patchDetailBody, "pn-streak");
        // One row of lines per possible one, shown or hidden: the panel does
        // not grow with the note.
        _patchLineRows = new VisualElement[lines];
        _patchLines = new Text[lines];
        for (int i = 0; i < lines; i++)
        {
            _patchLineRows[i] = Box(_patchDetailBody, "pn-line");
            Panel(_patchLineRows[i], "pn-bullet");
            _patchLines[i] = Text(_patchLineRows[i], "pn-line-text", "");
        }

        VisualElement row2 = Box(page.Root, "menu-row pn-row");
        KeyTag(AddButton(page, row2, "Retour", Back, "hs-back").Root, "ÉCHAP");

        // Placed for the width the screen has, not the one it got at build time.
        page.Root.RegisterCallback<GeometryChangedEvent>(e => LayoutPatch(e.newRect.width));
    }

    private void LayoutPatch(float width)
    {
        // Geometry can report NaN or a tiny width before the first real layout. Those passes are
        // ignored.
        if (float.IsNaN(width) || width < 100) return;
        // The body keeps 48 units each side, up to PatchWidthMax, and is centred. At 1280 wide
        // with a larger cap, w is 1184 and left is 48.
        float w = Mathf.Min(PatchWidthMax, width - 96f);
        _patchBody.style.left = (width - w) * 0.5f;
        _patchBody.style.width = w;
        _patchList.style.width = width < HomeCompactBelow ? PatchListCompact : PatchListWidth;
    }

    private void ShowPatch(Page page)
    {
        // Setting _patchShown to -1 forces the first entry to be filled on the next refresh.
        // Clearing ByKeys keeps the initial SetFocus from counting as a keyboard pick.
        _patchPick = 0;
        if (_patchShown >= 0) _patchEntries[_patchShown].Root.RemoveFromClassList("pn-entry--picked");
        _patchShown = -1;
        page.ByKeys = false;
        SetFocus(page, 0);
        _patchFocus = page.Focus;
        // Opening the collection is seeing the latest notes: the badge clears
        // here, once, and is counted back only by a note that comes out.
        Profile profile = _loop.Profile;
        // The profile is saved only when the seen version actually changes.
        if (profile.PatchSeen != PatchNotes.Latest.Version)
        {
            profile.PatchSeen = PatchNotes.Latest.Version;
            _loop.Save();
        }
    }

    /// <summary>A click reads the same as Enter does: the note it shows, so the
    /// keyboard order and the mouse pick never disagree about what is on screen.</summary>
    private void PickPatch(int index) => _patchPick = index;

    private void RefreshPatch(Page page)
    {
        if (page.Focus != _patchFocus)
        {
            _patchFocus = page.Focus;
            // Only keyboard focus moves the pick; pointer focus waits for a click. Focus past the
            // entries lands on the back button and picks nothing.
            if (page.ByKeys && page.Focus < _patchEntries.Length) _patchPick = page.Focus;
        }
        if (_patchPick != _patchShown) FillPatch(_patchPick);
        // The detail slide replays from the last fill, so every new pick slides in.
        Slide(_patchDetailBody, Time.unscaledTime - _patchChangeAt, 0f, 0.3f, 40f, 0f);
    }

    private void FillPatch(int index)
    {
        if (_patchShown >= 0) _patchEntries[_patchShown].Root.RemoveFromClassList("pn-entry--picked");
        _patchShown = index;
        _patchEntries[index].Root.AddToClassList("pn-entry--picked");
        _patchChangeAt = Time.unscaledTime;

        PatchNote note = PatchNotes.All[index];
        SetText(_patchVersion, "VERSION " + note.Version);
        SetText(_patchDate, note.Date.ToUpperInvariant());
        SetText(_patchTitle, note.Title.ToUpperInvariant());
        for (int i = 0; i < _patchLines.Length; i++)
        {
            bool shown = i < note.Lines.Length;
            _patchLineRows[i].EnableInClassList("hidden", !shown);
            if (shown) SetText(_patchLines[i], note.Lines[i]);
        }
    }

    /// <summary>Everything the collection will ever show.</summary>
    private static IEnumerable<string> PatchTexts()
    {
        yield return "NOTES DE PATCH";
        yield return "VERSION";
        foreach (PatchNote note in PatchNotes.All)
        {
            yield return note.Version + " " + note.Title + " " + note.Title.ToUpperInvariant()
                + " " + note.Date.ToUpperInvariant();
            foreach (string line in note.Lines) yield return line;
        }
    }

    public View Current => _view;

    /// <summary>The loop and the shared assets reach the menus here, and every
    /// screen is built into a document of its own.</summary>
    public void Init(GameLoop loop, VisualAssets assets, AudioPlayer sounds)
    {
        _loop = loop;
        _sounds = sounds;
        _assets = assets;
        // Without the panel settings or style sheet nothing is built, and _container stays null.
        if (assets.HudPanel == null || assets.HudStyle == null) return;

        GameObject host = new("Menus");
        host.transform.SetParent(transform, false);
        // Keeping the object inactive means the UIDocument is enabled only once its panelSettings
        // is assigned.
        host.SetActive(false);
        UIDocument doc = host.AddComponent<UIDocument>();
        doc.panelSettings = assets.HudPanel;
        doc.sortingOrder = 10f;
        host.SetActive(true);

        _container = doc.rootVisualElement;
        // The full-screen root must not catch pointer events itself; only the pages do.
        _container.pickingMode = PickingMode.Ignore;
        _container.style.position = Position.Absolute;
        _container.style.left = _container.style.top = _container.style.right = _container.style.bottom = 0;
        _container.styleSheets.Add(assets.HudStyle);
        _container.AddToClassList("menus");

        // The backdrop behind the home screen, first in the tree: every screen
        // draws above it.
        BuildHomeBackdrop();
        BuildTitle();
        BuildTree();
        BuildOptions();
        BuildPause();
        BuildSummary();
        BuildMulti();
        BuildLobby();
        BuildNetPause();
        BuildHeroes();
        BuildLibrary();
        BuildPatchNotes();
        BuildInventory();

        // Added last, the sparks draw above every page.
        _sparks = new UiSparks();
        _container.Add(_sparks);

        // GameLoop may already be in the state a pause menu will then reflect
        // (a paused run bootstrapped, and this runs before _loop.Update).
        _phase = loop.Phase;

        // A launch request can ask for a screen right at the start.
        string open = loop.Launch?.Screen;
        // Unrecognised screen names leave the opening view as it is.
        if (open == "arbre") _sub = View.Tree;
        else if (open == "options") _sub = View.Options;
        else if (open == "inventaire") _sub = View.Inventory;
        else if (open == "guide") { _sub = View.Library; _libFamily = LibGuide; }
    }

    private void OnDestroy()
    {
        // A key rebind in progress is cancelled so it does not outlive the menus.
        if (_loop != null && _loop.Input != null) _loop.Input.CancelRebind();
        if (_shade != null) Destroy(_shade);
        if (_homeShadeLow != null) Destroy(_homeShadeLow);
    }

    private Page NewPage(View view, string classes)
    {
        // Each page starts hidden, and the slot for its view is replaced if the view is built
        // again.
        Page page = new() { Root = Box(_container, "menu hidden " + classes) };
        _pages[(int)view] = page;
        return page;
    }

    private Item AddButton(Page page, VisualElement parent, string text, Action activate,
        out Text label, string classes = "")
    {
        Item item = new() { Root = Panel(parent, "menu-button " + classes) };
        label = Text(item.Root, "menu-button-text bold-i", text);
        item.Activate = activate;
        page.Items.Add(item);
        return item;
    }

    private Item AddButton(Page page, VisualElement parent, string text, Action activate, string classes = "")
        => AddButton(page, parent, text, activate, out _, classes);

    // ---- Writing -----------------------------------------------------------
    // One helper per shape of things the screens are made of, so each screen
    // declares its content instead of spelling out divs and spans.
    private static Text Stat(VisualElement parent, string caption, string classes = "")
    {
        VisualElement box = Box(parent, "menu-stat " + classes);
        Text value = Text(box, "menu-stat-value bold-i", "");
        Text(box, "caption", caption);
        return value;
    }

    private static Text Heading(VisualElement parent, string text)
    {
        // Headings in the display type, with the streak under them.
        Text heading = Text(parent, "menu-heading display", text.ToUpperInvariant());
        Panel(parent, "heading-streak");
        return heading;
    }

    // ---- Pause -------------------------------------------------------------

    private void BuildPause()
    {
        Page page = NewPage(View.Pause, "menu--dim menu--center");
        Plate panel = Panel(page.Root, "menu-panel");
        Heading(panel, "Pause");
        VisualElement col = Box(panel, "menu-col");
        AddButton(page, col, "Reprendre", () => _loop.Resume());
        AddButton(page, col, "Inventaire", () => Open(View.Inventory));
        AddButton(page, col, "Options", () => Open(View.Options));
        AddButton(page, col, "Abandonner la run", Abandon, out _abandonText);
        _pauseHint = Text(panel, "menu-hint hint", PauseHint);
    }

    // ---- Summary -----------------------------------------------------------

    private void BuildSummary()
    {
        Page page = NewPage(View.Summary, "menu--dim menu--center");
        _sumTitle = Heading(page.Root, "");

        VisualElement columns = Box(page.Root, "summary-columns");

        Plate summary = Panel(columns, "summary");

        VisualElement grid = Box(summary, "summary-stats");
        // The stat boxes are created in this order, and _sumStats is indexed the same way.
        string[] headers = { "VAGUE", "TEMPS", "NIVEAU", "ÉLIMINÉS", "ÉLITES", "BOSS" };
        _sumStats = new Text[headers.Length];
        for (int i = 0; i < headers.Length; i++)
            _sumStats[i] = Stat(grid, headers[i], "menu-stat--center");

        _sumShards = Text(summary, "summary-shards display", "");
        _sumDetail = Text(summary, "hint", "");
        // The run's portrait sits between the shard line and the record lines.
        BuildSummaryHero(summary);
        _sumRecord = Text(summary, "summary-record bold-i hidden", "");
        _sumMission = Text(summary, "summary-mission bold-i hidden", "");
        _sumTotal = Text(summary, "summary-total", "");
        _sumNet = Text(summary, "menu-notice summary-net hidden", "");

        // ---- Right column: where the damage came from ----------------------
        // A table of damage by source, with its share and its kills.
        Plate damage = Panel(columns, "damage");
        VisualElement head = Box(damage, "damage-head");
        Text(head, "damage-title bold-i", "DÉGÂTS");
        _dmgTotal = Text(head, "damage-total semi-i", "");

        VisualElement hRow = Box(damage, "damage-row damage-row--head");
        Text(hRow, "caption damage-name", "SOURCE");
        Box(hRow, "damage-bar");
        Text(hRow, "caption damage-value", "DÉGÂTS");
        Text(hRow, "caption damage-share", "PART");
        Text(hRow, "caption damage-kills", "TUÉS");

        // The rows are made once, up to MaxDamageRows, and stay hidden until filled.
        _dmgRows = new DamageRow[MaxDamageRows];
        for (int i = 0; i < MaxDamageRows; i++)
        {
            DamageRow row = new() { Root = Box(damage, "damage-row hidden") };
            row.Name = Text(row.Root, "damage-name semi-i", "");
            row.Bar = new Meter();
            row.Bar.AddToClassList("damage-bar");
            row.Root.Add(row.Bar);
            row.Value = Text(row.Root, "damage-value bold-i", "");
            row.Share = Text(row.Root, "damage-share semi-i", "");
            row.Kills = Text(row.Root, "damage-kills semi-i", "");
            _dmgRows[i] = row;
        }
        _dmgEmpty = Text(damage, "hint damage-empty hidden", "Aucun dégât infligé.");

        VisualElement row2 = Box(page.Root, "menu-row");
        AddButton(page, row2, "Arbre de compétences", () => Open(View.Tree), "menu-button--row");
        AddButton(page, row2, "Rejouer", Replay, out _replayText, "menu-button--row");
        AddButton(page, row2, "Menu", ToMenu, out _menuText, "menu-button--row");
    }
}
