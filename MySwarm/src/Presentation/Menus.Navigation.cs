/*
 * Builds the skill-tree and options pages and runs menu navigation every frame. LateUpdate asks
 * Resolve which view the game loop's phase and the remembered sub-page `_sub` call for, switches
 * pages through Show when the answer changes, refreshes the visible page, then routes mouse,
 * confirm, pause and directional input to that page's items. Each item carries an Activate or
 * Adjust callback that Press, Change and Move act on, and each page keeps its own Focus index and
 * Shown flag. Two-press confirmations keep an armed-until time on unscaled time, and the
 * end-of-run summary fills its stats and a sorted damage table from the finished world.
 */
using System;
using MySwarm.App;
using MySwarm.Meta;
using MySwarm.Net;
using MySwarm.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using Time = UnityEngine.Time;

namespace MySwarm.Presentation
{
    public sealed partial class Menus : MonoBehaviour
    {
        /// <summary>
        /// Builds the tree page once: a shard counter, the connecting lines, one tag per branch,
        /// one card per node with a pip per rank, the detail panel with its preview table, and the
        /// button row. Nothing is positioned here; RefreshTree places the cards, tags, detail and
        /// counter once it knows the panel width.
        /// </summary>
        void BuildTree()
        {
            Page page = NewPage(View.Tree, "menu--dim menu--full");
            page.Root.Add(new Backdrop());
            Heading(page.Root, "Arbre de compétences").AddToClassList("menu-heading--long");
            _shards = Box(page.Root, "shards");
            Panel(_shards, "shard-mark");
            _treeShards = Text(_shards, "shards-value bold-i", "");
            // The lines layer ignores pointer picking, so it never takes pointer events meant for
            // the cards drawn with it.
            _lines = new TreeLines { pickingMode = PickingMode.Ignore};
            _lines.AddToClassList("fill");
            page.Root.Add(_lines);

            for (int branch = 0; branch < SkillTree.BranchCount; branch++)                                                      // The three branch tags.
            {
                Plate tag = Panel(page.Root, "branch-tag");
                // RefreshTree finds the tags by an int in userData and places each one with
                // BranchLeft. Any other child of the page root that carries an int userData would
                // be moved as a tag too.
                tag.userData = branch;
                Text(tag, "branch-name bold-i", SkillTree.BranchNames[branch].ToUpperInvariant());
            }

            // Cards are indexed like SkillTree.All, so a node's index is the same in _nodes, in
            // the definition table and in the Item's Node field.
            _nodes = new NodeView[SkillTree.All.Length];
            for (int n = 0; n < SkillTree.All.Length; n++)
            {
                NodeDef def = SkillTree.All[n];
                NodeView view = new NodeView();
                view.Root = Panel(page.Root, def.Key ? "node node--key" : "node");
                Text(view.Root, "node-name bold-i", def.Name);
                VisualElement foot = Box(view.Root, "node-foot");
                VisualElement pips = Box(foot, "node-pips");
                // One pip per rank, up to MaxRank. A node with MaxRank 0 gets none.
                view.Pips = new VisualElement[def.MaxRank];
                for (int pip = 0; pip < def.MaxRank; pip++)
                {
                    view.Pips[pip] = Panel(pips, "node-pip");
                }

                view.Cost = Text(foot, "node-cost bold-i", "");
                _nodes[n] = view;

                // The loop variable is copied because a C# for-loop variable is shared across
                // iterations; capturing `n` would make every card buy the last node.
                int node = n;
                // The non-negative Node marks the item as a tree card. Press skips its click
                // because Buy plays its own sound, and RefreshTree reads Node from the focused
                // item to choose what the detail panel shows.
                Item item = new Item { Root = view.Root, Node = n, Activate = () => Buy(node) };
                page.Items.Add(item);
            }

            _detail = Panel(page.Root, "detail");                                                           // The selected card's name, rank and effect.
            VisualElement detailMain = Box(_detail, "detail-main");
            VisualElement detailTop = Box(detailMain, "detail-top");
            _detailName = Text(detailTop, "detail-name bold-i", "");
            _detailRank = Text(detailTop, "detail-rank", "");
            _detailText = Text(detailMain, "detail-text", "");
            _detailState = Text(detailMain, "detail-state", "");

            _preview = Panel(_detail, "preview");
            _preview.style.width = TreeLayout.PreviewWidth;
            VisualElement previewHead = Box(_preview, "preview-head");
            _previewTitle = Text(previewHead, "preview-title bold-i", "");
            _previewNow = Text(previewHead, "preview-column semi-i", "ACTUEL");
            _previewNext = Text(previewHead, "preview-column preview-column--next semi-i", "SUIVANT");
            _previewText = Text(_preview, "preview-text regular", "");
            // A fixed pool of TreePreview.MaxLines rows, each with a label, a before value, an
            // arrow and an after value, is created here once.
            _previewLines = new PreviewLine[TreePreview.MaxLines];
            for (int line = 0; line < _previewLines.Length; line++)
            {
                PreviewLine view = new PreviewLine();
                view.Root = Box(_preview, "preview-line");
                view.Label = Text(view.Root, "preview-label regular", "");
                view.Before = Text(view.Root, "preview-before semi-i", "");
                view.Arrow = new GlyphElement(GlyphKind.Arrow);
                view.Arrow.AddToClassList("preview-arrow");
                view.Root.Add(view.Arrow);
                view.After = Text(view.Root, "preview-after bold-i", "");
                _previewLines[line] = view;
            }

            VisualElement treeRow = Box(page.Root, "menu-row menu-row--tree");
            // The reset item and its label are kept so that RefreshTree can switch the button off
            // when no rank is spent and swap in the confirm text while a reset is armed.
            _resetItem = AddButton(page, treeRow, "Réinitialiser", ResetTree, out _resetText, "menu-button--row");
            AddButton(page, treeRow, "Retour", Back, "menu-button--row");
            // From the title screen, Play goes to the hero pick first. In any other phase it
            // starts a run directly.
            AddButton(page, treeRow, "Jouer", () =>
            {
                if (_loop.Phase == GamePhase.Title)
                {
                    OpenHeroes();
                }
                else
                {
                    _loop.StartRun();
                }
            }, "menu-button--row");
        }

        /// <summary>
        /// With arrows, the value label sits between a left arrow, kept as Less, and a right arrow.
        /// A click left of the value's centre steps -1 and anywhere else steps +1. Without arrows,
        /// the value sits inside a key box; the key rows pass a null adjust, so a click or confirm
        /// presses them instead of changing them.
        /// </summary>
        Item AddOption(Page page, VisualElement parent, string label, Action<int> adjust, bool arrows)  // arrows: a row you change with arrows (value between them).
        {
            Item item = new Item();
            item.Root = Panel(parent, "option");
            Text(item.Root, "option-label", label);
            VisualElement value = Box(item.Root, "option-value");
            if (arrows)
            {
                item.Less = new ArrowElement(false);
                item.Less.AddToClassList("option-arrow");
                value.Add(item.Less);
                item.Value = Text(value, "option-text bold-i", "");
            }
            else
            {
                item.KeyBox = Panel(value, "option-key");
                item.Value = Text(item.KeyBox, "option-key-text semi", "");
            }

            // The right arrow is added after the value, so the order reads less, value, more. It
            // isn't stored, because any click that doesn't land left of the value's centre counts
            // as +1.
            if (arrows)
            {
                ArrowElement more = new ArrowElement(true);
                more.AddToClassList("option-arrow");
                value.Add(more);
            }

            item.Adjust = adjust;
            page.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Items are added in reading order: the display column, the sound and comfort column, the
        /// nine key rows, the defaults button, then Back. Linear makes up and down walk that list
        /// instead of the screen geometry, so pressing down on the last row of one column lands on
        /// the top row of the next.
        /// </summary>
        void BuildOptions()
        {
            Page page = NewPage(View.Options, "menu--dim menu--full");
            page.Linear = true;
            page.Root.Add(new Backdrop());
            Heading(page.Root, "Options");
            VisualElement cols = Box(page.Root, "options");

            // The class is re-evaluated on every geometry change, so resizing the window across
            // OptionsCompactBelow switches the layout both ways.
            page.Root.RegisterCallback<GeometryChangedEvent>(e =>                                           // The compact layout below OptionsCompactBelow.
                cols.EnableInClassList("options--compact", e.newRect.width < OptionsCompactBelow));

            VisualElement left = Box(cols, "options-col");
            Text(left, "options-caption caption", "AFFICHAGE");
            // Each row forwards the step direction (-1 or +1) to the settings. The toggles ignore
            // it, so either arrow flips them.
            _optResolution = AddOption(page, left, "Résolution", settingsDir => _loop.Settings.StepResolution(settingsDir), true);
            _optMode = AddOption(page, left, "Mode", settingsDir => _loop.Settings.StepMode(settingsDir), true);
            _optVSync = AddOption(page, left, "Synchro verticale", settingsDir => _loop.Settings.ToggleVSync(), true);
            _optFps = AddOption(page, left, "Limite d'images", settingsDir => _loop.Settings.StepFpsCap(settingsDir), true);
            _optScale = AddOption(page, left, "Échelle de rendu", settingsDir => _loop.Settings.StepRenderScale(settingsDir), true);
            _optQuality = AddOption(page, left, "Qualité", settingsDir => _loop.Settings.StepQuality(settingsDir), true);
            VisualElement right = Box(cols, "options-col");
            Text(right, "options-caption caption", "SON");
            _optVolume = AddOption(page, right, "Volume général", settingsDir => _loop.Settings.StepVolume(settingsDir), true);
            _optEffects = AddOption(page, right, "Effets", settingsDir => _loop.Settings.StepEffects(settingsDir), true);
            _optMusic = AddOption(page, right, "Musique", settingsDir => _loop.Settings.StepMusic(settingsDir), true);
            Text(right, "options-caption caption", "CONFORT");
            _optShake = AddOption(page, right, "Secousses d'écran", settingsDir => _loop.Settings.ToggleShake(), true);
            _optFlashes = AddOption(page, right, "Flashs", settingsDir => _loop.Settings.ToggleFlashes(), true);
            _optNumbers = AddOption(page, right, "Nombres de dégâts", settingsDir => _loop.Settings.ToggleDamageNumbers(), true);
            _optPalette = AddOption(page, right, "Couleurs", settingsDir => _loop.Settings.StepPalette(settingsDir), true);
            VisualElement col2 = Box(cols, "options-col");
            Text(col2, "options-caption caption", "TOUCHES");
            // Nine actions. The index `a` is used both for KeyMap.Names and for the action passed
            // to StartRebind, and each row's value label and key box are kept per action.
            _keyValues = new Label[9];
            _keyBoxes = new VisualElement[9];
            for (int a = 0; a < 9; a++)
            {
                int action = a;
                // No adjust callback, so a click or confirm reaches Press, and through Activate,
                // StartRebind for this action.
                Item item = AddOption(page, col2, KeyMap.Names[a], null, false);
                item.Activate = () => StartRebind(action);
                _keyValues[a] = item.Value;
                _keyBoxes[a] = item.KeyBox;
            }

            AddButton(page, col2, "Touches par défaut", ResetKeys, "menu-button--wide");
            Text(page.Root, "options-credits",
                "Musiques : « Tranquil Fields » et « Combat One » par Alexander Nakarada (creatorchords.com), « Wuxia » par PeriTune (peritune.com), sous licence CC BY 4.0. Nature : Quaternius. Personnages : KayKit.");
            _optionsHint = Text(page.Root, "menu-hint hint", "");
            VisualElement row = Box(page.Root, "menu-row menu-row--options");
            AddButton(page, row, "Retour", Back, "menu-button--row");
        }

        /// <summary>
        /// Called every LateUpdate. It returns the view to show and clears `_sub` wherever the
        /// phase rules it out. For example, in the title phase with a session set and no sub-page,
        /// it returns Lobby; with neither a session nor matchmaking, it returns Title.
        /// </summary>
        View Resolve()                                                                                      // Which menu is up, given the phase.
        {
            if (_loop.Phase != _phase)                                                                      // A new phase drops the previous screen's extra page (tree, options).
            {
                _phase = _loop.Phase;
                _sub = View.None;
            }

            switch (_loop.Phase)
            {
                case GamePhase.Title:
                    // The tree, options, library and figures are pages of their own, kept as
                    // `_sub` remembers them; otherwise what shows depends on the party: home
                    // alone, being put together, or the party itself.
                    if (_sub == View.Tree || _sub == View.Options || _sub == View.Heroes || _sub == View.Library || _sub == View.Patch)
                    {
                        return _sub;
                    }
                    if (_loop.Session != null)
                    {
                        return View.Lobby;
                    }
                    // The multiplayer screen stays up while matchmaking runs, even after `_sub`
                    // has been cleared.
                    return _sub == View.Multi || _loop.Matching != null ? View.Multi : View.Title;
                case GamePhase.Run when _loop.IsNetRun:                                                         // With friends there is no pause; this card shows only while the net menu is open.
                    // Closing the net menu clears `_sub`, so the next opening starts on the net
                    // pause card and not on the options page or inventory left open before.
                    if (!_loop.NetMenuOpen)
                    {
                        _sub = View.None;
                        return View.None;
                    }
                    return _sub == View.Options || _sub == View.Inventory ? _sub : View.NetPause;
                // Case guards are tested top to bottom: net runs are caught above and never reach
                // the pause cards. Running or debug-frozen shows no menu, and clearing `_sub`
                // means the next pause opens on the pause card itself.
                case GamePhase.Run when !_loop.Paused || _loop.DebugFrozen:
                    _sub = View.None;
                    return View.None;
                case GamePhase.Run:
                    // Options and the inventory open over the pause card.
                    return _sub == View.Options || _sub == View.Inventory ? _sub : View.Pause;
                // Any other phase, after a run, shows the summary, or the tree if it was opened
                // from there.
                default:
                    return _sub == View.Tree ? View.Tree : View.Summary;
            }
        }

        /// <summary>
        /// Only records the wish. The page appears on the next LateUpdate, and only if Resolve's
        /// case for the current phase accepts that `_sub`.
        /// </summary>
        public void Open(View view)
        {
            _sub = view;
        }

        void Back()
        {
            // Sub-pages return to the multiplayer screen while a session or matchmaking exists on
            // the title screen. Otherwise `_sub` becomes None and Resolve falls back to the home
            // screen.
            View multi = _loop.Phase == GamePhase.Title && (_loop.Session != null || _loop.Matching != null) ? View.Multi : View.None;
            switch (_view)
            {
                case View.Tree:
                    _sub = multi;
                    break;
                case View.Library:
                    _sub = multi;
                    break;
                case View.Patch:
                    _sub = multi;
                    break;
                case View.Inventory:
                    _sub = View.None;                                                                       // Closes straight back into the run.
                    break;
                case View.Heroes:
                    // Back discards a changed pick: the preview returns to the saved one.
                    _loop.PreviewHero(_loop.Profile.Hero);
                    _sub = multi;
                    break;
                case View.Options:
                    _loop.Input.CancelRebind();                                                             // Don't leave the game waiting for a key that somebody decided against.
                    _rebinding = -1;
                    // Saving here keeps any settings or bindings changed on the page.
                    _loop.Save();
                    _sub = multi;
                    break;
                case View.Pause:
                case View.NetPause:
                    // Resume ends the pause, and the next Resolve then returns None or the net-run
                    // answer.
                    _loop.Resume();
                    break;
                case View.Multi:
                    _loop.LeaveGame();
                    _loop.Save();
                    _sub = View.None;
                    break;
                case View.Lobby:
                    // Back on the lobby leaves nothing. It moves the focus to the last item of
                    // page 7.
                    SetFocus(_pages[7], _pages[7].Items.Count - 1);
                    break;
            }
        }

        /// <summary>
        /// Hides the current page, shows the new one and prepares it: one-off fills, focus
        /// placement and the reset of armed confirmations. It always records the view and flushes
        /// input, even when the new view is None.
        /// </summary>
        void Show(View view)
        {
            if (_view != View.None)
            {
                _pages[(int)_view].Root.AddToClassList("hidden");
            }

            if (view == View.Pause || view == View.NetPause)                                                 // A click as the pause opens; coming back from Options or the inventory isn't a new pause.
            {
                if (_view == View.None)
                {
                    Click();
                }
            }

            // Set when leaving a sub-page for something other than Tree, Options or Library. For
            // example, Options to Pause gives true, so the pause card keeps the focus it had; Tree
            // to Options gives false.
            bool sub_return = (_view == View.Tree || _view == View.Options || _view == View.Library || _view == View.Patch || _view == View.Inventory) && view != View.Tree && view != View.Options && view != View.Library;
            if (view == View.Lobby)
            {
                // While the lobby shows, `_sub` is Multi, so when the session ends Resolve falls
                // back to the multiplayer screen and not to the home screen.
                _sub = View.Multi;
            }

            if (view == View.Multi && _view != View.Lobby)                                                      // Entering the multiplayer screen resets it, except when coming back from the lobby.
            {
                OpenMulti();
            }

            _view = view;
            // Only the tree, options, library, heroes, lobby and inventory pages count as
            // full-screen for the loop.
            _loop.FullScreenMenu = view == View.Tree || view == View.Options || view == View.Library || view == View.Heroes || view == View.Lobby || view == View.Inventory;
            // One LateUpdate of input is skipped and pending input is flushed, so the press that
            // changed the view isn't read again by the new page.
            _skipInput = 1;
            _loop.Input.Flush();
            if (view == View.None)
            {
                return;
            }

            Page page = _pages[(int)view];
            page.Root.RemoveFromClassList("hidden");
            _abandonArmedUntil = _resetArmedUntil = _leaveArmedUntil = _netLeaveArmedUntil = 0f;                          // A double press never survives the screen it was opened on.
            switch (view)
            {
                case View.Summary:
                    FillSummary();
                    break;
                case View.Heroes:
                    ShowHeroes(page);
                    break;
                case View.Lobby:
                    ShowLobby();
                    if (!sub_return)
                    {
                        SetFocus(page, 0);
                    }
                    break;
                case View.Library:
                    ShowLibrary(page);
                    break;
                case View.Patch:
                    ShowPatch(page);
                    break;
                case View.Inventory:
                    ShowInventory(page);
                    break;
                case View.Title:
                    ShowHome(sub_return);
                    if (!sub_return)
                    {
                        SetFocus(page, 0);
                    }
                    break;
                case View.Tree:
                    // Sentinels so that RefreshTree redraws the cards and the detail panel on its
                    // first pass after opening.
                    _treeStamp = -1;
                    _detailNode = -2;
                    // The focus goes to the first node that can be bought now, or to node 0 if
                    // none can.
                    SetFocus(page, FirstOpenNode());
                    break;
                default:
                    if (!sub_return)                                                                        // Coming back from a sub-page, the focus stays on the item she went into.
                    {
                        SetFocus(page, 0);
                    }

                    break;
            }

            // Runs after the switch, whose default case already focused item 0. Item 0 is kept
            // when some node is affordable; otherwise the focus moves to item 1.
            if (view == View.Summary && !sub_return)
            {
                SetFocus(page, AnyAffordable() ? 0 : 1);                                                    // A purse that buys something puts the focus on the first button.
            }
        }

        /// <summary>
        /// An out-of-range index is ignored, which also covers empty pages. The old focused item
        /// must still be a valid index, because its class is removed before Focus changes. Setting
        /// focus always makes it visible.
        /// </summary>
        void SetFocus(Page page, int index)
        {
            if (index < 0 || index >= page.Items.Count)
            {
                return;
            }

            page.Items[page.Focus].Root.RemoveFromClassList("menu-item--focus");
            page.Focus = index;
            page.Items[index].Root.AddToClassList("menu-item--focus");
            page.Shown = true;
        }

        void LateUpdate()                                                                                   // After the panel's own update, so widths and world bounds are current.
        {
            // No menu work happens until the container, the loop and its world all exist.
            if (_container == null || _loop == null || _loop.World == null)
            {
                return;
            }

            if (_sparks != null)
            {
                // Unscaled time keeps the sparks moving while the game is paused with a zero time
                // scale.
                _sparks.Tick(Time.unscaledDeltaTime);
            }

            View view = Resolve();
            // The home art refreshes every frame, whatever view is up.
            RefreshHomeArt();
            if (view != _view)
            {
                Show(view);
            }

            if (_view == View.None)
            {
                return;
            }

            Page page = _pages[(int)_view];
            switch (_view)
            {
                case View.Title:
                    RefreshTitle(page);
                    break;
                case View.Tree:
                    RefreshTree(page);
                    break;
                case View.Options:
                    RefreshOptions();
                    break;
                case View.Pause:
                    RefreshPause();
                    break;
                case View.Multi:
                    RefreshMulti(page);
                    break;
                case View.Lobby:
                    RefreshLobby(page);
                    break;
                case View.NetPause:
                    RefreshNetPause();
                    break;
                case View.Summary:
                    RefreshSummary();
                    break;
                case View.Heroes:
                    RefreshHeroes(page);
                    break;
                case View.Library:
                    RefreshLibrary(page);
                    break;
                case View.Patch:
                    RefreshPatch(page);
                    break;
                case View.Inventory:
                    RefreshInventory(page);
                    break;
            }

            InputReader input = _loop.Input;
            // While a key is being rebound, the menu reads no input at all.
            if (input.Rebinding)
            {
                return;
            }

            if (_skipInput > 0)                                                                             // The key that opened the screen mustn't also press what it opened on.
            {
                _skipInput--;
                return;
            }

            // The mouse is converted into panel coordinates so it can be compared with the items'
            // worldBound rectangles.
            Vector2 mouse = CardPanelLayout.ToPanel(input.MousePixel, Screen.height);
            int under = -1;
            // The first item in list order whose bound contains the mouse wins. Switched-off
            // items, and items whose clip pane doesn't contain the mouse, are skipped.
            for (int i = 0; i < page.Items.Count; i++)
            {
                Item candidate = page.Items[i];
                if (candidate.Off)
                {
                    continue;
                }

                if (candidate.Clip != null && !candidate.Clip.worldBound.Contains(mouse))                   // A clipped list only counts the part you can see; rows outside the pane mustn't swallow the mouse.
                {
                    continue;
                }

                Rect bound = candidate.Root.worldBound;
                if (i == page.Focus && page.Shown)                                                          // The focused item's bound reaches a little further.
                {
                    // Panel y grows downward, so the focused item's bound grows by FocusShift to
                    // the left and toward the bottom.
                    bound.xMin -= FocusShift;
                    bound.yMax += FocusShift;
                }

                if (bound.Contains(mouse))
                {
                    under = i;
                    break;
                }
            }

            // The threshold is squared: the mouse must move more than 0.5 panel units in a frame.
            // A still mouse leaves keyboard focus alone, even while it rests over another item.
            if ((mouse - _lastMouse).sqrMagnitude > 0.25f)                                                  // The mouse has to move to take over.
            {
                if (under >= 0)
                {
                    page.ByKeys = false;
                    Aim(page, under);
                }
                else
                {
                    // Moving the mouse off every item hides the focus, but Focus is kept so keys
                    // can bring it back.
                    HideFocus(page);
                }
            }

            _lastMouse = mouse;

            // Reads the focused item, so page.Focus must index a real item on every page reaching
            // this point.
            Item focused = page.Items[page.Focus];
            if (focused.Field != null && !input.ConfirmPressed && !input.PausePressed && EditField(focused.Field, input))
            {
                return;                                                                                     // Typing isn't navigating; Enter confirms and Escape leaves the field, so both fall through.
            }

            if (input.ClickPressed)                                                                         // A click goes to the item under the mouse.
            {
                if (under < 0)
                {
                    return;
                }

                Item item = page.Items[under];
                if (item.Adjust != null)                                                                    // Option rows change from their arrows; the click decides which side, by where it landed.
                {
                    Change(item, item.Less != null && mouse.x < item.Value.worldBound.center.x ? -1 : 1);
                }
                else
                {
                    Press(item);
                }

                return;
            }

            // On the listed pages, Pause plays a click before going back. On Title, Lobby and
            // Summary it goes back silently, and Back has no case for Title or Summary, so nothing
            // else happens there.
            if (input.PausePressed)
            {
                if (_view == View.Tree || _view == View.Options || _view == View.Pause || _view == View.NetPause || _view == View.Multi || _view == View.Heroes || _view == View.Library
                    || _view == View.Patch || _view == View.Inventory)
                {
                    Click();
                }

                Back();
                return;
            }

            if (input.ConfirmPressed)                                                                       // Confirm activates the focused item, or steps a row's value.
            {
                // Confirm first makes a hidden focus visible again, then acts on the item, whether
                // or not the focus had been shown.
                ShowFocus(page);
                if (focused.Adjust != null)
                {
                    Change(focused, 1);
                }
                else
                {
                    Press(focused);
                }

                return;
            }

            // On an option row, left and right step the value instead of moving the focus, with
            // NavX as the direction.
            if (input.NavX != 0 && focused.Adjust != null)
            {
                ShowFocus(page);
                Change(focused, input.NavX);
                return;
            }

            if (input.NavX != 0 || input.NavY != 0)
            {
                // The first directional press while the focus is hidden only brings it back, with
                // the hover sound, and doesn't move it.
                if (!page.Shown)
                {
                    ShowFocus(page);
                    Hover();
                }
                else
                {
                    Move(page, input.NavX, input.NavY);
                }
            }
        }

        /// <summary>
        /// Switched-off items and items without an action are ignored. Quiet items get neither the
        /// click nor the sparks; tree nodes get the sparks without the click.
        /// </summary>
        void Press(Item item)
        {
            if (item.Off || item.Activate == null)
            {
                return;
            }

            if (item.Node < 0 && !item.Quiet)                                                               // Nodes sound their own purchase in Buy.
            {
                Click();
            }

            if (!item.Quiet)
            {
                Sparkle(item);
            }

            item.Activate();
        }

        /// <summary>
        /// Change plays the click and calls Adjust without checking it; callers only reach it for
        /// items whose Adjust is set.
        /// </summary>
        void Change(Item item, int dir)
        {
            if (item.Off)
            {
                return;
            }

            Click();
            item.Adjust(dir);
        }

        /// <summary>
        /// Both sounds are skipped when no sound player is set.
        /// </summary>
        void Click()
        {
            if (_sounds != null)
            {
                _sounds.Play(Sfx.Menu, 0f, 1f, 1f);
            }
        }

        void Hover()
        {
            if (_sounds != null)
            {
                _sounds.Play(Sfx.Hover, 0f, 1f, 1f);
            }
        }

        void Aim(Page page, int index)                                                                      // Hover, so it is heard once per new target, not every frame it is seen.
        {
            // Re-aiming at the focused, visible item does nothing, so hovering over it for many
            // frames plays the sound only once.
            if (index == page.Focus && page.Shown)
            {
                return;
            }

            SetFocus(page, index);
            Hover();
        }

        void HideFocus(Page page)                                                                           // The focus goes away; she pressed nothing, so no sound.
        {
            if (!page.Shown || page.Items.Count == 0)
            {
                return;
            }

            // Focus keeps its value so ShowFocus can restore the same item later.
            page.Items[page.Focus].Root.RemoveFromClassList("menu-item--focus");
            page.Shown = false;
        }

        void ShowFocus(Page page)                                                                           // Brings back the focus where it was left.
        {
            if (page.Shown || page.Items.Count == 0)
            {
                return;
            }

            SetFocus(page, page.Focus);
        }

        void Sparkle(Item item)                                                                             // The element is the item; the rectangle its bound.
        {
            if (_sparks == null)
            {
                return;
            }

            Plate plate = item.Root as Plate;                                                               // A chamfered card carries its own corners into the burst.
            _sparks.Burst(item.Root.worldBound, SparkTint, plate != null ? plate.Slant : 0, plate != null ? plate.Cut : 0);
        }

        void Move(Page page, int dx, int dy)                                                                // Keys and sticks: the nearest item in the direction held.
        {
            page.ByKeys = true;
            if (page.Linear && dy != 0)                                                                     // A column of rows steps to the next enabled row.
            {
                // A positive dy means up, so the index decreases. For example, with Focus 3 and dy
                // -1 (down), indices 4, 5 and on are tried until one isn't switched off. The walk
                // stops at either end without wrapping.
                for (int i = page.Focus - dy; i >= 0 && i < page.Items.Count; i -= dy)
                {
                    if (!page.Items[i].Off)
                    {
                        Aim(page, i);
                        return;
                    }
                }

                return;
            }

            // Each candidate is measured from the focused item's centre. `ahead` is the distance
            // along the pressed direction, and horizontal takes precedence when both axes are
            // held; `across` is the sideways offset.
            Vector2 from = page.Items[page.Focus].Root.worldBound.center;
            int best = -1;
            float bestScore = float.MaxValue;
            for (int i = 0; i < page.Items.Count; i++)
            {
                if (i == page.Focus || page.Items[i].Off)
                {
                    continue;
                }

                Vector2 delta = page.Items[i].Root.worldBound.center - from;
                float ahead = dx != 0 ? delta.x * dx : -delta.y * dy;
                float across = dx != 0 ? Mathf.Abs(delta.y) : Mathf.Abs(delta.x);
                if (ahead < 4)                                                                              // Not ahead — nothing to step to.
                {
                    continue;
                }

                // For example, pressing right with one candidate at (+100, +10) and another at
                // (+60, +30) gives scores 140 and 180, so the farther but straighter one wins.
                float score = ahead + across * 4;                                                           // Straight ahead beats diagonal.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            // With nothing ahead, the focus stays where it is.
            if (best >= 0)
            {
                Aim(page, best);
            }
        }

        void RefreshPause()
        {
            // The label shows the confirm text only while the abandon is armed.
            SetText(_abandonText, Time.unscaledTime < _abandonArmedUntil ? "Confirmer l'abandon" : "Abandonner la run");
            SetText(_pauseHint, _loop.World != null && _loop.World.Config.Demo ? DemoPauseHint : PauseHint);
        }

        /// <summary>
        /// Two presses: the first arms the button for ConfirmSeconds and the second, inside that
        /// window, ends the run. Show disarms it whenever the view changes.
        /// </summary>
        void Abandon()
        {
            if (Time.unscaledTime < _abandonArmedUntil)
            {
                _loop.EndRun();
                return;
            }

            _abandonArmedUntil = Time.unscaledTime + ConfirmSeconds;
        }

        /// <summary>
        /// Runs once per showing of the summary page, from Show. Net runs fill their extra block;
        /// solo runs hide it.
        /// </summary>
        void FillSummary()
        {
            RunSummary r = _loop.Summary;
            _sumTitle.text = _loop.World.Player.Dead ? "TU ES TOMBÉ" : "RUN ABANDONNÉE";
            if (_loop.IsNetRun)
            {
                FillNetSummary();
            }
            else
            {
                _sumNet.EnableInClassList("hidden", true);
            }

            _sumStats[0].text = r.Wave.ToString();
            // Integer division by 60 truncates before the value goes to Hud.Clock.
            _sumStats[1].text = Hud.Clock(r.Ticks / 60);
            _sumStats[2].text = r.Level.ToString();
            _sumStats[3].text = r.Kills.ToString();
            _sumStats[4].text = r.Elites.ToString();
            _sumStats[5].text = r.Bosses.ToString();
            _sumShards.text = "+" + r.Shards + " Éclats";
            // The breakdown shows 2 per wave counted by Rewards.WavesCleared, 20 per boss and 1
            // per elite. For example, two bosses read "Boss +40".
            _sumDetail.text = "Vagues +" + (2 * Rewards.WavesCleared(r.Wave)) + "     Boss +" + (20 * r.Bosses) + "     Élites +" + r.Elites;
            _sumRecord.text = "Nouveau record : vague " + r.Wave;
            _sumRecord.EnableInClassList("hidden", !r.NewBestWave);
            int done = 0;
            // Counts the set bits among the first Missions.Count bits of the mask; a mask of 0b101
            // gives 2.
            for (int i = 0; i < Missions.Count; i++)
            {
                if ((r.MissionsDone & (1 << i)) != 0)
                {
                    done++;
                }
            }

            // One mission uses the singular text; more use the count followed by the plural text.
            // The line is hidden when no mission was done.
            _sumMission.text = done == 1 ? MissionDoneText : done + MissionsDoneText;
            _sumMission.EnableInClassList("hidden", done == 0);
            _sumTotal.text = "Éclats disponibles : " + _loop.Profile.Shards;
            FillSummaryHero(r, _loop.World.Config != null && _loop.World.Config.Demo);
            FillDamage(_loop.World);
        }

        // What the run did: every source that landed, most first. Weapons, casts and effects each carry
        // their own tone, so they never blur together.
        static string DamageTone(DamageSource source)
        {
            // Shots are tested first and the named spells next, so neither can fall into the
            // weapon or effect tone, whatever WeaponOf returns for them.
            if (source == DamageSource.Shot)
            {
                return "damage-row--shot";
            }

            if (source == DamageSource.Fireball || source == DamageSource.FireBurst || source == DamageSource.Meteor || source == DamageSource.Slam)
            {
                return "damage-row--spell";                                                                  // A cast tints as the cast does, whatever hand took the kill.
            }

            // A source with no weapon (WeaponOf below 0) takes the effect tone.
            return DamageSources.WeaponOf(source) < 0 ? "damage-row--effect" : "damage-row--weapon";
        }

        /// <summary>
        /// Collects sources 1 to 20 that dealt at least 0.5, kept in descending order in _dmgOrder,
        /// which must hold twenty entries. Each source is inserted at its place as it is found. The
        /// comparison is strict, so ties keep source order: damages 50, 80, 80 for sources 1, 2, 3
        /// end as 2, 3, 1.
        /// </summary>
        void FillDamage(World w)
        {
            int count = 0;
            for (int source = 1; source < 21; source++)                                                     // Nothing (value 0) isn't a source; everything that landed anything is.
            {
                if (w.DamageBy[source] < 0.5)
                {
                    continue;
                }

                int at = count++;
                while (at > 0 && w.DamageBy[_dmgOrder[at - 1]] < w.DamageBy[source])                        // Insertion into the live rows: twenty entries, no sort worth naming.
                {
                    _dmgOrder[at] = _dmgOrder[at - 1];
                    at--;
                }

                _dmgOrder[at] = source;
            }

            double total = w.DamageDealt;
            // The largest source sets the scale, so its bar is full and a source with half its
            // damage gets a half bar. The fallback of 1 only applies when no row is shown.
            double top = count > 0 ? w.DamageBy[_dmgOrder[0]] : 1;
            _dmgTotal.text = count > 0 ? StatText.Big(total) + " au total" : "";
            _dmgEmpty.EnableInClassList("hidden", count > 0);
            // Only as many sources as there are rows can be listed; rows past the count are
            // hidden.
            for (int r = 0; r < _dmgRows.Length; r++)
            {
                DamageRow row = _dmgRows[r];
                bool shown = r < count;
                row.Root.EnableInClassList("hidden", !shown);
                if (!shown)
                {
                    continue;
                }

                DamageSource src = (DamageSource)_dmgOrder[r];
                double dealt = w.DamageBy[_dmgOrder[r]];
                row.Name.text = DamageSources.Name(src, w.Kind);
                row.Value.text = StatText.Big(dealt);
                row.Share.text = StatText.Format((float)(dealt / total), StatUnit.Percent);
                row.Kills.text = StatText.Big(w.KillsBy[_dmgOrder[r]]);
                row.Bar.Snap((float)(dealt / top));                                                          // The bar lands on its width at once.
                string tone = DamageTone(src);
                // The tone class is swapped only when it differs, removing the row's previous tone
                // first, so a reused row never carries two tones.
                if (tone != row.Tone)
                {
                    if (row.Tone != null)
                    {
                        row.Root.RemoveFromClassList(row.Tone);
                    }

                    row.Tone = tone;
                    row.Root.AddToClassList(tone);
                }
            }
        }

        /// <summary>
        /// Scans the nodes in order and stops at the first buyable one; FirstOpenNode runs the same
        /// scan but returns that node's index, or 0 when none is buyable.
        /// </summary>
        bool AnyAffordable()                                                                                // Whether any node can be bought with the Éclats in hand.
        {
            for (int i = 0; i < SkillTree.All.Length; i++)
            {
                if (SkillTree.Check(_loop.Profile, i) == BuyCheck.Yes)
                {
                    return true;
                }
            }

            return false;
        }

        int FirstOpenNode()
        {
            for (int i = 0; i < SkillTree.All.Length; i++)
            {
                if (SkillTree.Check(_loop.Profile, i) == BuyCheck.Yes)
                {
                    return i;
                }
            }

            return 0;
        }

        /// <summary>
        /// A successful purchase plays the pickup sound, saves the profile and forces the tree to
        /// redraw. A refused one plays the menu sound with different arguments and changes nothing.
        /// </summary>
        void Buy(int node)
        {
            if (SkillTree.Buy(_loop.Profile, node))
            {
                if (_sounds != null)                                                                       // The Éclats spent: a pickup's voice.
                {
                    _sounds.Play(Sfx.CardChosen, 0f, 1f, 1f);
                }

                _loop.Save();
                _treeStamp = -1;
            }
            else if (_sounds != null)
            {
                _sounds.Play(Sfx.Menu, 0f, 0.7f, 0.75f);
            }
        }

        /// <summary>
        /// The same two-press pattern as Abandon. The confirming press resets the ranks, saves,
        /// disarms the button and forces a redraw.
        /// </summary>
        void ResetTree()
        {
            if (Time.unscaledTime < _resetArmedUntil)
            {
                SkillTree.Reset(_loop.Profile);
                _loop.Save();
                _resetArmedUntil = 0f;
                _treeStamp = -1;
            }
            else
            {
                _resetArmedUntil = Time.unscaledTime + ConfirmSeconds;
            }
        }

        void RefreshTree(Page page)
        {
            Profile pr = _loop.Profile;
            // The panel width in reference units. On a 16:9 screen it comes to 16/9 of RefHeight.
            float width = Screen.width * CardPanelLayout.RefHeight / Screen.height;
            // Layout is redone only when that width moves by more than half a unit. It places the
            // cards, the branch tags, the detail panel and the shard counter, and it resets the
            // lines.
            if (Mathf.Abs(width - _treeWidth) > 0.5f)                                                       // Centred on whatever width the panel really has.
            {
                _treeWidth = width;
                for (int n = 0; n < _nodes.Length; n++)
                {
                    Place(_nodes[n].Root, TreeLayout.NodeRect(n, width));
                }

                foreach (VisualElement child in page.Root.Children())
                {
                    if (child.userData is int branch)
                    {
                        Place(child, new Rect(TreeLayout.BranchLeft(branch, width), TreeLayout.HeaderTop, TreeLayout.BranchWidth, 40));
                    }
                }

                float left = (width - TreeLayout.TotalWidth) * 0.5f;
                Place(_detail, new Rect(left, TreeLayout.DetailTop, TreeLayout.TotalWidth, TreeLayout.DetailHeight));
                // The shard counter sits at the right edge of the tree area, PatchListCompact
                // wide.
                Place(_shards, new Rect(left + TreeLayout.TotalWidth - PatchListCompact, 84, PatchListCompact, 60));
                _lines.Set(width, pr.Ranks);
            }

            // The reset button is off whenever no rank is spent.
            bool spent = SkillTree.Spent(pr.Ranks) > 0;
            _resetItem.Off = !spent;
            _resetItem.Root.EnableInClassList("menu-item--off", !spent);
            SetText(_resetText, Time.unscaledTime < _resetArmedUntil ? "Confirmer" : "Réinitialiser");
            // A stamp mixing shards earned, ranks spent and every rank. For example, 10 earned, 3
            // spent and ranks [1, 0] give 40993, then 1270784, then 39394304. When it matches the
            // last stamp, the cards and lines aren't touched.
            int stamp = pr.ShardsEarned * 4099 + SkillTree.Spent(pr.Ranks);
            for (int i = 0; i < pr.Ranks.Length; i++)
            {
                stamp = stamp * 31 + pr.Ranks[i];
            }

            if (stamp != _treeStamp)
            {
                _treeStamp = stamp;
                SetText(_treeShards, pr.Shards + " Éclats");
                for (int n = 0; n < _nodes.Length; n++)
                {
                    RefreshNode(pr, n);
                }

                _lines.Set(width, pr.Ranks);
            }

            // The detail panel is rebuilt when the focus moves to another item or the stamp
            // changes. Whatever Node value the focused item holds, buttons included, is passed on.
            int node = page.Items[page.Focus].Node;
            if (node != _detailNode || stamp != _detailStamp)
            {
                _detailNode = node;
                _detailStamp = stamp;
                RefreshDetail(pr, node);
            }
        }
    }
}
